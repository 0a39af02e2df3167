using Security.Context;
using Security.P4536;
using Security.P4536.Data;
using System;

namespace DORLERIA.Security.Groups
{
    /// <summary>
    /// provides group certificate serializer
    /// </summary>
	public class GroupCertificateSerializer : GroupCertificateSerializerBase
    {
		#region Initialization

		/// <summary>
		/// Initializes a new instance of the <see cref="GroupCertificateSerializer" /> class.
		/// </summary>
        public GroupCertificateSerializer(Func<string, ISecurityContext> resolver)
        {
            // A null resolver throws here, so ResolveSigner can call it without a check.
            Resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        }

        #endregion
        #region Public Interface

        /// <summary>
        /// get certificate resolver
        /// </summary>
        public Func<string, ISecurityContext> Resolver { get; }

        /// <summary>
        /// resolve a signer
        /// </summary>
        /// <param name="sigref">signer reference</param>
        /// <returns>certificate</returns>
        protected override System.Security.Cryptography.X509Certificates.X509Certificate2 ResolveSigner(GroupSignerReference sigref)
        {
            System.Security.Cryptography.X509Certificates.X509Certificate2 r = null;

            var username = sigref.UserName;

            // The resolver may return null, in which case no certificate is returned.
            var security = Resolver(username);

            if (security != null)
            {
                r = security.GetX509Certificate2(false);
            }

            return r;
        }

		#endregion
	}
}
