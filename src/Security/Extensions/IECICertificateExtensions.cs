using Security.ECIC.Elements;
using Security.Interfaces;
using Security.Interfaces.Certificates;
using System;
using System.Linq;

namespace Security.Extensions
{
    using Common;
    using Security.Exceptions;
    using Security.ECIC.Elements;
    using Security.Interfaces.Certificates;


    /// <summary>
    /// implement, share common certificate extensions for ECIC class.
    /// </summary>
    public static class IECICertificateExtensions
    {
        /// <summary>
        /// determine the explicit certificate class.
        /// </summary>
        /// <exception cref="CertificateFormatException"></exception>
        public static ECICertificateClass GetCertificateClass(this IECICertificate ecic)
        {
            // Only the leaf's constraints are read, so a class constraint on a parent entry is
            // ignored. Last() throws on an empty chain.
            var classConstraint = ecic.Chain.Last().Constraints
                .OfType<ClassConstraint>().GetEnumerator();

            // lookup class constraints, but only 1 allowed.
            if (classConstraint.MoveNext() == false)
            {
                return ECICertificateClass.unspecified;
            }

            ClassConstraint c = classConstraint.Current;
            // A second class constraint is a format error; the first one is not taken by default.
            if (classConstraint.MoveNext() == true)
            {
                throw new CertificateFormatException("E2392-03: trust certificate malformed, found multiple class-constraints.");
            }

            // parse/interpret class identifier, return directly.
            ECICertificateClass cclass;
            // Enum.TryParse is case-sensitive by default and also accepts numeric strings, e.g.
            // "1", even when no member has that value. A null identifier fails here and reaches
            // the throw below.
            if (Enum.TryParse(c.ClassIdentifier, out cclass))
            {
                return cclass;
            }

            // otherwise not supported.
            throw new CertificateFormatException("E2392-04: trust certificate malformed, class-constraint " + c.ClassIdentifier.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
        }
    }
}
