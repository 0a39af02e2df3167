using System;
using System.Security.Cryptography.X509Certificates;

using global::Security.P4536;
using global::Security.P4536.Data;

using DRATAVEL.Network.Abstract;

namespace DRATAVEL.Security
{
    /// <summary>
    /// Host APplication cluster group certificate validator instnace that resolves
    /// group certificates using the CUBE host lookup service.
    /// </summary>
    internal class CubeGroupCertificateValidator : GroupCertificateSerializerBase
    {
        /// <summary>
        /// <see cref="IFunctionCallContext"/> supervisor instance for this application;
        /// required to make certificate lookups.
        /// </summary>
        public IFunctionCallContext FCC { get; }

        /// <summary>
        /// Create <see cref="CubeGroupCertificateValidator"/> instance.
        /// </summary>
        /// <param name="fcc">Super-user <see cref="IFunctionCallContext"/> for the application.</param>
        /// <exception cref="ArgumentNullException">FCC argument is required.</exception>
        public CubeGroupCertificateValidator(IFunctionCallContext fcc)
        {
            // A null context is rejected here so that every signer lookup has a data-access path.
            FCC = fcc ?? throw new ArgumentNullException(nameof(fcc));
        }

        /// <summary>
        /// Resolve signer certificates using the CUBE host service.
        /// </summary>
        /// <param name="sigref">Signer reference.</param>
        /// <returns>X509Certificate2 public certificate for the signer.</returns>
        protected override X509Certificate2 ResolveSigner(GroupSignerReference sigref)
        {
            // Throws ApplicationException when no loadable X.509 certificate is found; it never
            // returns null.
            return CubeHostCertificateResolver.LookupCertificate(FCC, sigref);
        }
    }
}
